/*
 * Samples 2D classic Perlin noise at a point on a circle, so the value loops as angle goes round:
 * 0 and 2π land on the same point.
 */
using Unity.Mathematics;
using static Unity.Mathematics.math;

namespace ValdeDor.Common.Utilities.ProceduralGeneration
{
    public static class Noise
    {
        // see https://math.stackexchange.com/questions/359268/mapping-function-or-code-from-1d-noise-to-2d-circular-noise
        public static float Circular(float angle, float radius = 1, float2 center = default)
        {
            float2 angleCoords = new(
                cos(angle),
                sin(angle)
            );
            // Unit-circle point scaled and shifted, e.g. angle π, radius 3, center (10,0) gives
            // about (7,0); a larger radius crosses more noise per turn.
            float2 coords = angleCoords * radius + center;
            return noise.cnoise(coords);
        }
    }
}
