namespace ValdeDor.Common.Assets.Types.Sparks.Entities
{
    /// <summary>
    /// This erases objects which have an erasable component attached
    /// </summary>
    /// <remarks>
    /// Used for:
    ///     - Deleting lines
    /// </remarks>
    public class Eraser : Entity
    {
        /// <summary>
        /// Destroys any collider object that carries Erasable, and only while the eraser is held.
        /// </summary>
        public class Comp_Eraser : UnityEngine.MonoBehaviour
        {
            public bool IsGrabbed = false;

            public void OnTriggerEnter(UnityEngine.Collider other)
            {
                if (!IsGrabbed) return;
                if (other.gameObject.GetComponent<Erasable>())
                {
                    // The whole object is destroyed, so a pen stroke disappears completely as soon
                    // as it is touched.
                    UnityEngine.Object.Destroy(other.gameObject);
                }
            }
        }

        protected override void Initialize()
        {
            base.Initialize();
            var comp = Actor.AddComponent<Comp_Eraser>();
            var trt = GetTrait<ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits.TraitGrabbable>();
            trt.OnGrabbed += () => { comp.IsGrabbed = true; };
            trt.OnDropped += () => { comp.IsGrabbed = false; };
        }
        /// <summary>
        /// This should be on an object which we can erase
        /// </summary>
        public class Erasable : UnityEngine.MonoBehaviour { }
    }
}
