/*
 * Reads and writes a UI actor's 2D position. It uses the container's local space when the spark is
 * contained in something, and the RectTransform's anchored position otherwise.
 */
using ValdeDor.Common.Assets.Types.Chapters;
using UnityEngine;

namespace ValdeDor.Common.Assets.Types.Sparks.Elements.Libraries.Traits
{
    public class TraitLocalPosition2D : TraitPosition
    {
        private readonly Spark _spark;
        public TraitLocalPosition2D(Spark spark) : base(spark)
        {
            _spark = spark;
        }

        protected override Vector2 OnGet()
        {
            if (Actor == null)
            {
                return default;
            }

            // The actor's transform must be a RectTransform; the cast throws otherwise.
            var transformRect = (RectTransform)Actor.transform;

            if (_spark.ContainedIn != null)
            {
                // Converts the world position into the container's space, and the Vector2
                // conversion drops z.
                return _spark.ContainedIn.ContainerTransform.InverseTransformPoint(transformRect.position);
            }
            
            var anchoredPosition = transformRect.anchoredPosition;
            return new Vector2(anchoredPosition.x, anchoredPosition.y);
        }

        protected override void OnSet(Vector2 value)
        {
            var transformRect = (RectTransform)Actor.transform;
            if (_spark.ContainedIn != null)
            {
                // Widens the value to z = 0 in container space before converting it back to world
                // space.
                var lcl3 = (Vector3)value;
                transformRect.position = _spark.ContainedIn.ContainerTransform.TransformPoint(lcl3);
            }
            else
            {
                transformRect.anchoredPosition = new Vector3(value.x, value.y, 0);
            }
            OnChanged?.Invoke();
        }
    }
}
